/*
 * Serves HTTP endpoints under api/delegation that list, inspect, create, update and delete roles,
 * and that return role templates, report filters and a check of board items missing from a role's
 * record. Most reads join the static caches of DelegationProfileManager with
 * ConfigurationProfileServiceIdMap rows fetched through DBService. A role therefore appears only
 * when it is mapped to a service that is enabled, or that is in the caller's product list. Service
 * ids are folded to their root product id, so child services share their root's role lists. Writes
 * hand deserialized JSON to DelegationProfileManager. Several endpoints log exceptions and return
 * null, partial data or an error response instead of throwing.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Zalmevan.Configurations.Entities.ApiResponse;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    /// <summary>
    /// Every action below also carries the class-level AllowSuperAdminOnly attribute as well as its
    /// own route.
    /// </summary>
    [ApiController]
    [Route("api/delegation")]
    [AllowSuperAdminOnly]
    public class DelegationController: ControllerBase
    {
        /// <summary>
        /// Lists the roles
        /// </summary>
        /// <param name="categorize"></param>
        /// <param name="moduleType"></param>
        /// <returns></returns>
        [AcceptVerbs("GET")]
        [Route("roles/list")]
        public object ListRoles(bool categorize = false, ModuleType moduleType = ModuleType.Reader | ModuleType.Manager)
        {
            // The whole body runs inside the scope returned by DelegationContext.App, which is
            // disposed when the method returns, including the early return of partial lists after
            // an exception.
            using (DelegationContext.App)
            {
                // Flat list of role entries, returned when categorize is false.
                var list = new List<Dictionary<string, object>>();
                // One entry per enabled service, with grouped dropdown options, returned when
                // categorize is true.
                var categorizedList = new List<Dictionary<string, object>>();
                try
                {
                    // Only enabled services count, both for the role-to-service query and for the
                    // per-product buckets seeded below.
                    var enabledMicroServices = ServiceStatus.CurrentStatus().Where(x => x.isEnabled).ToList();
                    // Fetches role-to-service mappings with ManagementProfileType 1 for the
                    // enabled service ids; a cached role with no row here is skipped by the loop
                    // below.
                    var roleRecords = DBService.FetchDatabaseItems<ConfigurationProfileServiceIdMap>(
                        Restrictions.And(
                            Restrictions.Eq(nameof(ConfigurationProfileServiceIdMap.ManagementProfileType), 1),
                            Restrictions.In(nameof(ConfigurationProfileServiceIdMap.ServiceId),
                                enabledMicroServices.Select(x => x.ServiceId).ToArray())
                        )).ToList();

                    // Holds default Reader roles per root product id; it feeds the Reader tab of
                    // "roles".
                    var permissionsDict = new Dictionary<int, List<Dictionary<string, object>>>();
                    // Holds default Manager and Reader|Manager roles; it feeds the Manager tab of
                    // "roles".
                    var defaultManagerDict = new Dictionary<int, List<Dictionary<string, object>>>();
                    // Holds custom (non-default) roles, plus default roles of any other combined
                    // type; it feeds the Custom tab of "roles".
                    var customRoleDict = new Dictionary<int, List<Dictionary<string, object>>>();
                    // Per root product, this holds the scope options built from ScopeInfoCache; it
                    // feeds "scope".
                    var moduleTypeDict = new Dictionary<int, List<object>>();
                    // Default Resources roles; feeds the Default tab of "virtualScope".
                    var defaultManagerRoleDict = new Dictionary<int, List<object>>();
                    // Custom Resources roles; feeds the Custom tab of "virtualScope".
                    var customDefaultManagerRoleDict = new Dictionary<int, List<object>>();

                    // Maps a service id to the scope types it owns; each value is later cast to
                    // List<int>. A missing entry becomes an empty map, so no scope type finds a
                    // service.
                    var configurations = MicroserviceLogicalData.Get(DelegationControl.logicalDataKey) ?? new Dictionary<int,object>();

                    foreach (var microService in enabledMicroServices)
                    {
                        // Child services share their root product's key, so a root and its
                        // children write into the same bucket lists.
                        var productId = microService.isRootProduct ? microService.ServiceId : microService.RootProductId;
                        permissionsDict[productId] = new List<Dictionary<string, object>>();
                        defaultManagerDict[productId] = new List<Dictionary<string, object>>();
                        customRoleDict[productId] = new List<Dictionary<string, object>>();
                        moduleTypeDict[productId] = new List<object>();
                        defaultManagerRoleDict[productId] = new List<object>();
                        customDefaultManagerRoleDict[productId] = new List<object>();
                    }

                    // Sorting puts custom roles first, newest creationTime first, and default
                    // roles after them by ascending profileId. Custom roles all share the
                    // profileId key 0. Default roles all share DateTime.MinValue as their time
                    // key.
                    foreach (var configurationProfileInfo in DelegationProfileManager.RoleCache.Values
                                 .Where(r => !r.isInternal && !r.isDeprecated).OrderBy(x => x.isDefault ? 1 : 0).ThenBy(x => x.isDefault ? x.profileId : 0).ThenByDescending(x => x.isDefault ? DateTime.MinValue : x.creationTime))
                    {
                        // A role is kept only when it has a mapping row and is a management
                        // profile.
                        if (roleRecords.Any(x => x.ManagementProfileId == configurationProfileInfo.profileId) &&
                            configurationProfileInfo.profileType == (int)ConfigurationProfileType.ManagementProfile)
                        {
                            // If a role maps to several services, only the first mapping row
                            // decides its serviceId.
                            var dbMicroService = roleRecords.First(x => x.ManagementProfileId == configurationProfileInfo.profileId);
                            var roleDetails = new Dictionary<string, object>();
                            // This stores the root product id, so the entry lands in the same
                            // bucket the seeding loop created for that service.
                            roleDetails["serviceId"] = MicroserviceConfigCache.GetMicroserviceById(dbMicroService.ServiceId).isRootProduct
                                ? dbMicroService.ServiceId
                                : MicroserviceConfigCache.GetMicroserviceById(dbMicroService.ServiceId).RootProductId;

                            // Subset check: the OR leaves the requested flags unchanged only if
                            // every flag of the role is already requested. With the default
                            // Reader|Manager, Reader or Manager roles pass, and Resources roles do
                            // not.
                            if ((int)configurationProfileInfo.moduleType > 0 &&
                                (moduleType | configurationProfileInfo.moduleType) == moduleType)
                            {
                                roleDetails["id"] = configurationProfileInfo.profileId;
                                roleDetails["value"] = configurationProfileInfo.profileId;
                                roleDetails["name"] = configurationProfileInfo.name;
                                roleDetails["description"] = configurationProfileInfo.description;
                                roleDetails["isDefault"] = configurationProfileInfo.isDefault;
                                roleDetails["moduleType"] = configurationProfileInfo.moduleType;
                                // roleDetails is the same object added to both the flat list and a
                                // tab bucket, so the icon fields added below also appear in the
                                // flat list.
                                list.Add(roleDetails);

                                // This is the Custom bucket unless a branch below picks a default
                                // tab.
                                var roleGroupDict = customRoleDict;
                                if (configurationProfileInfo.moduleType == ModuleType.Reader && configurationProfileInfo.isDefault)
                                {
                                    roleGroupDict = permissionsDict;
                                }
                                else if ((configurationProfileInfo.moduleType == ModuleType.Manager ||
                                          configurationProfileInfo.moduleType == (ModuleType.Reader | ModuleType.Manager)) &&
                                         configurationProfileInfo.isDefault)
                                {
                                    roleGroupDict = defaultManagerDict;
                                }
                                else if (!configurationProfileInfo.isDefault)
                                {
                                    // Only custom roles get icon fields: Reader roles get the eye
                                    // icon, and every other type gets the manager icon.
                                    roleDetails["iconClass"] = configurationProfileInfo.moduleType == ModuleType.Reader
                                        ? "custom-icon-eye-bold"
                                        : "custom-icon-assign-manager-mgmt";
                                    roleDetails["iconTitle"] = configurationProfileInfo.moduleType == ModuleType.Reader
                                        ? "Reader"
                                        : "Management role";
                                }

                                var roleServiceId = (int)roleDetails["serviceId"];
                                // If no list exists for this service id yet, one is created, so
                                // the Add below cannot miss a key.
                                if (roleGroupDict.NotContainsKey(roleServiceId))
                                    roleGroupDict[roleServiceId] = new List<Dictionary<string, object>>();
                                roleGroupDict[roleServiceId].Add(roleDetails);
                            }

                            // Resources roles are handled apart from the moduleType filter above.
                            // They reach "virtualScope" even when Resources was not requested,
                            // because their serviceId was set before that filter.
                            if ((int)configurationProfileInfo.moduleType > 0 &&
                                configurationProfileInfo.moduleType == ModuleType.Resources)
                            {
                                var resourceServiceId = (int)roleDetails["serviceId"];
                                var resourceRoleDict = customDefaultManagerRoleDict;
                                if (configurationProfileInfo.isDefault)
                                {
                                    resourceRoleDict = defaultManagerRoleDict;
                                }

                                // Indexes straight into the list seeded for each enabled root
                                // product in the first loop.
                                resourceRoleDict[resourceServiceId].Add(new Dictionary<string, object>()
                                {
                                    ["id"] = configurationProfileInfo.profileId,
                                    ["name"] = configurationProfileInfo.name,
                                    ["value"] = configurationProfileInfo.profileId,
                                    ["description"] = configurationProfileInfo.description,
                                    ["moduleType"] = configurationProfileInfo.moduleType
                                });
                            }
                        }
                    }

                    foreach (int scopeType in ScopeInfoCache.Scopes)
                    {
                        // Finds the first service whose configured list holds this scope type. If
                        // none does, FirstOrDefault yields a default pair whose Key is 0.
                        int serviceId = configurations.FirstOrDefault(x => ((List<int>)x.Value).Contains(scopeType)).Key;
                        var defaultScopes =  ScopeInfoCache.GetEnumerator(scopeType);
                        // The first pass finds every FriendlyName that occurs more than once
                        // within this scope type.
                        HashSet<string> nameCheck = new HashSet<string>();
                        HashSet<string> duplicateScopePool = new HashSet<string>();

                        foreach (var kv in defaultScopes)
                        {
                            if (!nameCheck.Add(kv.FriendlyName))
                            {
                                duplicateScopePool.Add(kv.FriendlyName);
                            }
                        }

                        // Skips scope types with no owning service, or whose owner is not a seeded
                        // root product id.
                        if (serviceId == 0 || moduleTypeDict.NotContainsKey(serviceId))
                            continue;
                      
                        foreach (var scope in defaultScopes)
                        {
                            string scopeName = scope.FriendlyName;

                            //Duplicate Naming
                            if (duplicateScopePool.Contains(scope.FriendlyName))
                            {
                                // A clashing display name gets the internal name added. Two scopes
                                // both named "Sales", with names A and B, become "Sales - A" and
                                // "Sales - B".
                                scopeName = scope.FriendlyName + " - " + scope.Name;
                            }

                            moduleTypeDict[serviceId].Add(
                                new Dictionary<string, object>()
                                {
                                    ["name"] = scopeName,
                                    ["value"] = scope.ScopeId,
                                    ["isDeleteScheduled"] = scope.IsDeleteScheduled,
                                    ["scopeType"]=scopeType,
                                });
                        }
                    }

                    // Each enabled service becomes one categorized entry. Its scope, virtualScope
                    // and roles lists are read by its root product id from the buckets filled above.
                    foreach (var service in enabledMicroServices)
                    {
                        // Lists are read by root product id, but "productId" below holds the
                        // service's own id, so a child service's entry shows its root's roles and
                        // scopes.
                        var productId = service.isRootProduct ? service.ServiceId : service.RootProductId;
                        categorizedList.Add(new Dictionary<string, object>()
                        {
                            ["productId"] = service.ServiceId,
                            ["serviceDetails"] = service,
                            ["scope"] = moduleTypeDict[productId],
                            ["virtualScope"] = new List<GroupedOptions>()
                            {
                                new GroupedOptions()
                                {
                                    // ConvertToType turns the List<object> buckets into lists of
                                    // dictionaries for the options property.
                                    tab = new AdvanceDropdownTab(RoleDropdownTabOptions.Default.Id,
                                        RoleDropdownTabOptions.Default.Label),
                                    options = ObjectUtil
                                        .ConvertToType<List<Dictionary<string, object>>>(
                                            defaultManagerRoleDict[productId])
                                },
                                new GroupedOptions()
                                {
                                    tab = new AdvanceDropdownTab(RoleDropdownTabOptions.Custom.Id,
                                        RoleDropdownTabOptions.Custom.Label),
                                    options = ObjectUtil.ConvertToType<List<Dictionary<string, object>>>(
                                        customDefaultManagerRoleDict[productId])
                                }
                            },
                            ["roles"] = new List<GroupedOptions>()
                            {
                                new GroupedOptions()
                                {
                                    // The Reader, Manager and Custom tabs take the three buckets
                                    // filled by the role loop.
                                    tab = new AdvanceDropdownTab(RoleDropdownTabOptions.Reader.Id,
                                        RoleDropdownTabOptions.Reader.Label),
                                    options = permissionsDict[productId]
                                },
                                new GroupedOptions()
                                {
                                    tab = new AdvanceDropdownTab(RoleDropdownTabOptions.Manager.Id,
                                        RoleDropdownTabOptions.Manager.Label),
                                    options = defaultManagerDict[productId]
                                },
                                new GroupedOptions()
                                {
                                    tab = new AdvanceDropdownTab(RoleDropdownTabOptions.Custom.Id,
                                        RoleDropdownTabOptions.Custom.Label),
                                    options = customRoleDict[productId]
                                },
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    // Any failure is logged, and whatever the lists hold so far is still returned.
                    Log.Exception(e);
                }

                // Which list is returned depends only on categorize; both are always built.
                return categorize ? categorizedList : list;
            }
        }

        /// <summary>
        /// Returns the detailed role rows for the roles table: users, restrictions and creator.
        /// Unlike ListRoles, it can filter by search text and by the caller's products.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("roles/listDetails")]
        public object ListRoleDetails(string? searchStr = null, bool includeAllEnabledServiceRoles = false,
            ModuleType moduleType = ModuleType.Reader | ModuleType.Manager)
        {
            // Used only when roles from every enabled service are wanted.
            var enabledMicroServices = ServiceStatus.CurrentStatus().Where(x => x.isEnabled).ToList();
            var roles = new List<Dictionary<string, object>>();
            var context = MicroserviceContext.GetCurrentContext();
            // If the caller's context contains the service found by that short name, the product
            // filter is widened to all enabled services.
            if (context.productIds.Any(x => x == MicroserviceConfigCache.GetMicroserviceByShortName("M365").ServiceId))
                includeAllEnabledServiceRoles = true;
            // Otherwise only the product ids of the current MicroserviceContext are queried.
            var enabledMicroServiceIds = includeAllEnabledServiceRoles
                ? enabledMicroServices.Select(x => x.ServiceId).ToList()
                : context.productIds;
            var roleRecords = DBService.FetchDatabaseItems<ConfigurationProfileServiceIdMap>(
                Restrictions.And(
                    Restrictions.Eq(nameof(ConfigurationProfileServiceIdMap.ManagementProfileType), 1),
                    Restrictions.In(nameof(ConfigurationProfileServiceIdMap.ServiceId),
                        enabledMicroServiceIds)
                )).ToList();

            // The moduleType subset filter and the same ordering as ListRoles are applied before
            // the loop: custom roles newest first, then default roles by id.
            foreach (var configurationProfileInfo in DelegationProfileManager.RoleCache.Values
                         .Where(r => !r.isInternal && !r.isDeprecated  && (int) r.moduleType > 0 &&
                                           (moduleType | r.moduleType) == moduleType)
                         .OrderBy(x => x.isDefault ? 1 : 0).ThenBy(x => x.isDefault ? x.profileId : 0).ThenByDescending(x => x.isDefault ? DateTime.MinValue : x.creationTime))
            {
                // Each role has its own try block, so a role that throws is logged with its JSON
                // and left out while the rest still go into the list.
                try
                {
                    var roleDetails = new Dictionary<string, object>();

                    //Skip if role is not mapped to a service
                    if (!roleRecords.Any(x => x.ManagementProfileType == configurationProfileInfo.profileType && x.ManagementProfileId == configurationProfileInfo.profileId))
                        continue;

                    // With a search string, a role is kept only when its name or description
                    // contains it, ignoring case.
                    if ((searchStr != null) && (configurationProfileInfo.name.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) < 0) && (configurationProfileInfo.description.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) < 0) )
                        continue;

                    roleDetails["id"] = configurationProfileInfo.profileId;
                    roleDetails["name"] = configurationProfileInfo.name;
                    roleDetails["description"] = configurationProfileInfo.description;
                    roleDetails["isDefault"] = configurationProfileInfo.isDefault;
                    roleDetails["moduleType"] = configurationProfileInfo.moduleType;

                    var usersCount = 0;

                    // Roles with no assignment entry get an empty set and a count of 0.
                    if (DelegationProfileManager.RoleAssignmentInfo.ContainsKey(configurationProfileInfo.profileId))
                    {
                        usersCount =
                            DelegationProfileManager.RoleAssignmentInfo[configurationProfileInfo.profileId].Count;
                        roleDetails["assignedUsers"] =
                            DelegationProfileManager.RoleAssignmentInfo[configurationProfileInfo.profileId];
                    }
                    else
                    {
                        roleDetails["assignedUsers"] = new HashSet<long>();
                    }

                    // The user count is turned into display text using the singular, plural and
                    // zero labels given.
                    roleDetails["assignment"] = ValueTransformer.ValueTransformer.CountTransformer(usersCount,
                        "User", "Users", "Unassigned");
                    // No ContainsKey guard here: a role without a restriction entry throws, and
                    // the per-role catch drops it.
                    roleDetails["restrictions"] = DelegationProfileManager.RoleRestrictionInfo[configurationProfileInfo.profileId];
                    roleDetails["addedTime"] = configurationProfileInfo.creationTime;
                    // A createdBy of 0 or less is shown as "System", with no technician lookup.
                    roleDetails["addedBy"] = configurationProfileInfo.createdBy > 0 ? AccountManager.GetTechnicianById(configurationProfileInfo.createdBy).displayName : "System";
                    var dbMicroService =
                        roleRecords.First(x =>
                            x.ManagementProfileId == configurationProfileInfo.profileId);
                    // As in ListRoles, this is the root product id of the first mapped service.
                    roleDetails["serviceId"] = MicroserviceConfigCache.GetMicroserviceById(dbMicroService.ServiceId).isRootProduct
                        ? dbMicroService.ServiceId
                        : MicroserviceConfigCache.GetMicroserviceById(dbMicroService.ServiceId).RootProductId;
                    roles.Add(roleDetails);
                }
                catch (Exception e)
                {
                    Log.Exception(e, configurationProfileInfo.ToJsonString(false) ?? "");
                }

            }

            // The view is recorded in the account audit trail for the current user after the list
            // is built, whether or not any role matched.
            AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.USER_MANAGEMENT, SubModulesEnum.ROLES, ActionName.View);

            // The rows are wrapped under the "delegation" key.
            return new Dictionary<string, object>(){{ "delegation", roles }};
        }

        [AcceptVerbs("GET")]
        [Route("roles/getConfiguration")]
        public object GetRoleConfiguration(int roleId)
        {
            // Returns the cached role and the values stored under key 1 and roleId in
            // MgmtProfileCache. An unknown roleId is not caught here.
            return new Dictionary<string, object>()
            {
                ["roleInfo"] = DelegationProfileManager.RoleCache[roleId],
                ["roleDetails"] = DelegationProfileManager.MgmtProfileCache[1][roleId].Values
            };
        }

        [AcceptVerbs("GET")]
        [Route("roles/template")]
        public object RolesTemplate(int? productId = null,
            ModuleType moduleType = ModuleType.Reader | ModuleType.Manager)
        {
            // With no productId given, the product id comes from the request header.
            if (!productId.HasValue) productId = MicroserviceConfigCache.SingleProductIdFromHeader();
            // Loads the templates for the product filtered by moduleType, then passes them through
            // GetModifyTemplateCache.
            return TemplateLoader
                .GetModifyTemplateCache(TemplateLoader.GetTemplatesByProductId(productId.Value, moduleType));
        }

        [AcceptVerbs("GET")]
        [Route("roles/isRoleNameAvailable")]
        public object IsRoleNameAvailable(string name)
        {
            // Returns true when IsGivenNameExist finds no ManagementProfileInfo with this name for
            // the arguments 0 and 1.
            return !ConfigurationProfileInfo.IsGivenNameExist<ManagementProfileInfo>(name, 0, 1);
        }

        [AcceptVerbs("POST")]
        [Route("roles/create")]
        public object CreateRole([FromBody] JObject paramsObject)
        {
            try
            {
                // The body needs both the "configurationProfileInfo" and "managementProfiles"
                // properties. Each one is reserialized to a string and then deserialized into its
                // typed form.
                var roleInfo = JsonConvert.DeserializeObject<ManagementProfileInfo>(paramsObject["configurationProfileInfo"].ToJsonString(false));
                var managementProfiles = JsonConvert.DeserializeObject<List<ManagementProfileDetail>>(
                    paramsObject["managementProfiles"].ToJsonString(false));
                // The result of CreateManagementProfile is returned as given.
                return DelegationProfileManager.CreateManagementProfile(roleInfo, managementProfiles);
            }
            catch (Exception e)
            {
                // A missing property or bad JSON throws, and the whole body is logged before the
                // method returns null.
                Log.Exception(e, paramsObject.ToJsonString(false));
            }

            return null;
        }

        [AcceptVerbs("POST")]
        [Route("roles/update")]
        public object UpdateRole([FromBody] JObject paramsObject)
        {
            try
            {
                // Same body shape as CreateRole; the role to change is named by the deserialized
                // profile info.
                var roleInfo = JsonConvert.DeserializeObject<ManagementProfileInfo>(paramsObject["configurationProfileInfo"].ToJsonString(false));
                var managementProfiles = JsonConvert.DeserializeObject<List<ManagementProfileDetail>>(
                    paramsObject["managementProfiles"].ToJsonString(false));
                // The result of UpdateManagementProfile is returned as given.
                return DelegationProfileManager.UpdateManagementProfile(roleInfo, managementProfiles);
            }
            catch (Exception e)
            {
                // On any failure the body is logged, and the method returns null instead of an
                // error response.
                Log.Exception(e, paramsObject.ToJsonString(false));
            }

            return null;
        }

        /// <summary>
        /// GET with a checkRoleAssignment flag: when the flag is true, the same checks run but
        /// nothing is deleted.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("roles/delete")]
        public ApiResponse DeleteRole(int roleId, bool checkRoleAssignment = false)
        {
            try
            {
                // Order of checks: the role must exist in the cache, must be neither default nor
                // internal, and must have no assigned users. Only then is a dry run answered or
                // the delete done.
                if (DelegationProfileManager.RoleCache.ContainsKey(roleId))
                {
                    var role = DelegationProfileManager.RoleCache[roleId];
                    if (!role.isDefault && !role.isInternal)
                    {
                        var membersCount = DelegationProfileManager.RoleAssignmentInfo.ContainsKey(roleId)
                            ? DelegationProfileManager.RoleAssignmentInfo[roleId].Count
                            : 0;
                        // The error response includes the set of assigned user ids, so the caller
                        // can show who still holds the role.
                        if (membersCount > 0)
                        {
                            return Error(
                                $"First remove '{role.name}' role from the already assigned users before deleting.",
                                DelegationProfileManager.RoleAssignmentInfo[roleId]);
                        }

                        if (checkRoleAssignment)
                        {
                            // Dry-run answer: the role could be deleted now, and Success is passed
                            // false as its second argument.
                            return Success("Good to go! this role was not assigned to any users", false);
                        }

                        // DeleteManagementProfile reports success as a bool, which is mapped to a
                        // success or generic error response.
                        return DelegationProfileManager.DeleteManagementProfile(roleId)
                            ? Success($"'{role.name}' role deleted successfully")
                            : Error($"Error while deleting role. Please contact {WebSiteLink.supportEmail} to troubleshoot.");
                    }

                    // Reached only for default or internal roles that exist in the cache.
                    Log.Error($"User tried to delete internal/default role - {DelegationProfileManager.RoleCache[roleId].name}");
                    return Error("You can't delete Default or Internal role!");
                }
                // The requested id and the whole role cache are both logged before the not-found
                // error is returned.
                Log.Error($"Role not found in cache roleId:{roleId}");
                Log.Error(
                    $"Role not found in cache cache:" +
                    $"{DelegationProfileManager.RoleCache.ToJsonString(true)}");
                return Error(
                    $"Unable to find the role. Please contact {WebSiteLink.supportEmail} to troubleshoot.");
            }
            catch (Exception e)
            {
                // Exceptions are logged with the roleId and fall through to the generic error
                // below.
                Log.Exception(e , $"RoleId: {roleId}");
            }

            return Error($"Error while deleting role. Please contact {WebSiteLink.supportEmail} to troubleshoot.");
        }

        /// <summary>
        /// Returns report filters for a delegation, read from the filter classes of the template
        /// type's delegation map.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("roles/{delegationId}/filters")]
        public object  Filters(int delegationId, TemplateType templateType = TemplateType.Roles, string? filterPersistentModel = null)
        {
            // A filterPersistentModel outside this delegation's class list returns null instead of
            // filters.
            if(filterPersistentModel != null && !TemplateLoader.Get(templateType).delegationFilterClasses[delegationId].Contains(filterPersistentModel))
                return null;
            // Without filterPersistentModel, every filter class of the delegation is used; with
            // it, only that one class.
            List<string> filterClasses = filterPersistentModel == null ? TemplateLoader.Get(templateType).delegationFilterClasses[delegationId] : new List<string> { filterPersistentModel };  

            // The ObjectClassToFilter rows link object classes to filter ids.
            var objectClasses = DBService.FetchDatabaseItems<ObjectClassToFilter>(Restrictions.In(nameof(ObjectClassToFilter.objectClass),filterClasses));
            var filterIds = new List<int>();
            foreach (var classToFilter in objectClasses)
            {
                filterIds.Add(classToFilter.filterId);
            }
            // Filters for the current user are fetched by id, and only those with an empty
            // persistentModel are kept.
            return ReportHelper.GetReportFilterByIds(DelegationContext.GetCurrentContext().userId,filterIds).Where(reportFilters=>reportFilters.persistentModel.IsNullOrEmpty());
      
        }
        
        [AcceptVerbs("GET")]
        [Route("roles/{delegationId}/filterClasses")]
        public object FilterClasses(int delegationId)
        {
            // Returns the filter category entry of the Roles template for this delegation id.
            return TemplateLoader.Get(TemplateType.Roles).delegationFilterCategory[delegationId];
        }
        /// <summary>
        /// Marked Obsolete. For a role, it counts board items of trackable feature types that have
        /// no BoardItemsByRoles row for the role.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getrolediff/{roleId}")]
        [Obsolete("moved to managementprofileinfo")]
        public object RoleDiff(int roleId,bool includeItems=false)
        {
            // Maps each feature type to the number of distinct item ids that have no row for the
            // role.
            var featureItemCount = new Dictionary<int, int>();
            // Filled only when includeItems is true: feature type, then item id, then the item.
            var featureItems = new Dictionary<int,Dictionary<int ,BoardItem>>();
            var hasFeatureIssue = false;
            var hasDelegationIssue = false;
            try
            {
                // Trackable delegations are those available for BoardItem whose
                // expandDelegationItems is set.
                var trackableDelegations = DelegationMapping.getAvaibleDelegationControlsForType(typeof(BoardItem)).Where(x=>DelegationManager.MapById[x].expandDelegationItems).ToArray();
                // Each delegation id is mapped to its feature type, and ids that map to 0 are
                // dropped.
                var featureTypes = trackableDelegations.Select(x => (int)DelegatedItemCache.GetFeatureTypeFromDelegationId(x)).Where(x=>x!=0).ToArray();
                var mp = ConfigurationProfileInfo.Get<ManagementProfileInfo>(roleId);
                // A role holding none of the trackable delegations is flagged as a delegation
                // issue, and no items are counted.
                if (!mp.managementProfiles.Any(x => trackableDelegations.Contains(x.delegationId)))
                {
                    hasDelegationIssue = true;
                }
                else
                {
                    // The queries below run inside an impersonated context built from the current
                    // user id and the role's management profiles, and it is disposed afterwards.
                    using (DelegationContext.ImpersonatedContext(DelegationContext.GetCurrentContext().userId,mp.managementProfiles,ImpersonationType.Logic))
                    {
                        // The subquery selects the (featureType, itemId) pairs already recorded
                        // for this role as a management profile.
                        var projectionSubQuery = DetachedCriteria
                            .For<BoardItemsByRoles>().SetProjection(Projections.ProjectionList()
                                .Add(Projections.Property("featureType"))
                                .Add(Projections.Property("itemId")))
                            .Add(Restrictions.Eq("profileId", roleId))
                            .Add(Restrictions.Eq("profileType",(int)ConfigurationProfileType.ManagementProfile));

                        // The "not in" test is applied to the pair (type, id) against those
                        // recorded pairs.
                        var multiPropExec =
                            new MultiPropertiesSubqueryExpression(new[] { "type" , "id" } , "not in" ,
                                projectionSubQuery,false);

                        // Items must be of a trackable feature type and not yet recorded for the
                        // role.
                        var junction = new Conjunction()
                            .Add(Restrictions.In("type",featureTypes))
                            .Add(multiPropExec);
                        // Groups by type and counts distinct ids, so each result row is {type,
                        // count}.
                        var proj = Projections.ProjectionList()
                            .Add(Projections.GroupProperty("type"))
                            .Add(Projections.CountDistinct("id"));
                        var featureLogicalTypes =
                            DBService.FetchDatabaseItemsByProjection<BoardItem>(junction, proj);
                        foreach (var tableCount in featureLogicalTypes)
                        {
                            // Each projection row arrives as object[]. For example, {3, 5} sets
                            // featureItemCount[3] = 5.
                            var tableCountItem = (object[])tableCount;
                            var logicalType = Convert.ToInt32(tableCountItem[0]);
                            var count = Convert.ToInt32(tableCountItem[1]);
                            if(featureItemCount.NotContainsKey(logicalType)) featureItemCount[logicalType] = count;
                            featureItemCount[logicalType] = count;
                        } 
                        // Any type with one or more unrecorded items sets hasFeatureIssue.
                        if (featureItemCount.Any(x => x.Value > 0))
                        {
                            hasFeatureIssue = true;
                            if (includeItems)
                            {
                                // The same junction fetches the full items, which are grouped by
                                // type and then keyed by id.
                                var features = DBService.FetchDatabaseItems<BoardItem>(junction);
                                foreach (var feature in features)
                                {
                                    if(featureItems.NotContainsKey(feature.type)) featureItems[feature.type] = new Dictionary<int, BoardItem>();
                                    featureItems[feature.type][feature.id] = feature;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged, and whatever counts and flags were set are still returned.
                Log.Exception(e);
            }

            // An anonymous object with the counts, the optional items and the two flags.
            return new
            {
                featureItemCount,
                featureItems,
                hasFeatureIssue,
                hasDelegationIssue
            };

        }
    }
}
