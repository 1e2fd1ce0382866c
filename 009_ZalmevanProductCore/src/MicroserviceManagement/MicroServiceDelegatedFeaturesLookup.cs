/*
 * Works out, for a scope given by a scope type and scope ID, which microservices are enabled,
 * which sync jobs they bring, and which delegation profile details belong to a set of services.
 * All data comes from MicroserviceConfigCache, the licence detail from MicroserviceManager, the
 * product-level install state from ServiceStatus and DelegationProfileManager's profile cache. A
 * service counts as enabled only if it is licensed for the scope and also installed at product
 * level. The other lookups build on GetAllMicroserviceItemsInfo, so each call recomputes the whole
 * list.
 */
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using System.Linq;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Log = Zalmevan.Common.Utils.Log;

namespace Zalmevan.ProductCore.MicroserviceManagement
{
    /// <summary>
    /// Abstract, with static lookups plus virtual activation hooks that derived classes may
    /// override.
    /// </summary>
    public abstract class MicroServiceDelegatedFeaturesLookup
    {
        /// <summary>
        /// Reads through to the cache on every access, so nothing is held here; the outer key is a
        /// plugin name.
        /// </summary>
        static IReadOnlyDictionary<string, Dictionary<Type, List<object>>> rawConfig
        {
            get { return MicroserviceConfigCache.GetRawConfig(); }
            set { }
        }

        /// <summary>
        /// Indexes by plugin name directly, so a name with no entry is not handled here and
        /// surfaces as the dictionary's own lookup failure.
        /// </summary>
        public static IReadOnlyDictionary<Type, List<object>> GetRawConfig(Plugin plugin) => rawConfig[plugin.name];

        /// <summary>
        /// Returns profile details grouped by delegationId: for each requested service it takes its
        /// sidebar delegation roles and copies every profile detail stored under key 1 and that
        /// role in MgmtProfileCache.
        /// </summary>
        internal static Dictionary<int, List<ManagementProfileDetail>> GetDelegationProfileDetailForProductIds(List<int> productServiceIds)
        {
            Dictionary<int, List<ManagementProfileDetail>> toReturn = new Dictionary<int, List<ManagementProfileDetail>>();
            foreach (var serviceitem in MicroserviceConfigCache.GetAllMicroservices())
            {
                // Each check scans the whole list; IDs in the list that match no known service are
                // simply ignored.
                if (productServiceIds.Contains(serviceitem.ServiceId))
                {
                    HashSet<int> delegationRoles = MicroserviceConfigCache.GetSideBarDelegationRoleIdsByServiceItemId(serviceitem.ServiceId);
                    // A service with no sidebar delegation roles adds nothing to the result.
                    if (delegationRoles == null || !delegationRoles.Any())
                        continue;
                    foreach (int SidebarDelegationRole in delegationRoles)
                    {
                        // A role missing from the cache is logged and skipped rather than failing
                        // the whole lookup.
                        if (DelegationProfileManager.MgmtProfileCache.ContainsKey(1) && DelegationProfileManager.MgmtProfileCache[1].ContainsKey(SidebarDelegationRole))
                            foreach (ManagementProfileDetail ProfileDetail in DelegationProfileManager.MgmtProfileCache[1][SidebarDelegationRole].Values)
                            {
                                // The copy is parsed and returned so that the cached instance
                                // stays unchanged.
                                ManagementProfileDetail ProfileDetailToAdd = ProfileDetail.CloneByJson();
                                ProfileDetailToAdd.Parse(null);
                                // Duplicates are kept: if two requested services share a role, the
                                // same detail is added twice under its delegationId.
                                if (toReturn.NotContainsKey(ProfileDetailToAdd.delegationId)) toReturn[ProfileDetailToAdd.delegationId] = new List<ManagementProfileDetail>();
                                toReturn[ProfileDetailToAdd.delegationId].Add(ProfileDetailToAdd);
                            }
                        else Log.Error($"{nameof(DelegationProfileManager.MgmtProfileCache)} does not contain {SidebarDelegationRole}");
                    }
                }
            }
            return toReturn;
        }


        /// <summary>
        /// Returns every known service with isEnabled set; for example, service 5 licensed for
        /// scope (2, 10) but not installed at product level comes back with isEnabled false and an
        /// errorInfo message.
        /// </summary>
        public static List<MicroserviceInfo> GetAllMicroserviceItemsInfo(int scopeType, int scopeId)
        {
            List<MicroserviceInfo> toReturn = new List<MicroserviceInfo>(MicroserviceConfigCache.GetAllMicroservices());

            MicroserviceLicenseDetail toEnable = MicroserviceManager.GetMicroserviceLicenses();
            HashSet<int> enabledForScope = new HashSet<int>();

            // An unknown scope type or scope ID leaves the set empty, so every service is reported
            // disabled.
            if (toEnable.enabledServiceByScopeId.ContainsKey(scopeType) && toEnable.enabledServiceByScopeId[scopeType].ContainsKey(scopeId))
                enabledForScope = toEnable.enabledServiceByScopeId[scopeType][scopeId];

            List<MicroserviceInfo> everyMicroserviceWithEnableStatus = new List<MicroserviceInfo>();
            foreach (MicroserviceInfo item in toReturn)
            {
                // Deep-copied so that setting isEnabled and errorInfo does not change the cached
                // MicroserviceInfo objects.
                MicroserviceInfo microserviceItem = item.DeepCopy();
                microserviceItem.isEnabled = enabledForScope.Any(x => x == item.ServiceId);
                // Installation overrides licensing: a licensed service that is not installed is
                // turned off.
                if (microserviceItem.isEnabled && !ServiceStatus.IsEnabled(microserviceItem.ServiceId))
                {
                    Log.Info($"\"{item.DisplayName}\" disabled due to that service not installed for product level.");
                    microserviceItem.isEnabled = false;
                    microserviceItem.errorInfo = $"\"{item.DisplayName}\" disabled due to that service not installed for product level.";
                }

                everyMicroserviceWithEnableStatus.Add(microserviceItem);
            }
            return everyMicroserviceWithEnableStatus;
        }

        public static List<string> GetAllSyncJobNamesForsync(int scopeType, int scopeId)
        {
            List<string> toReturn = new List<string>();
            List<MicroserviceInfo> microserviceItems = GetEnabledMicroserviceItems(scopeType, scopeId);
            foreach (MicroserviceInfo _enabledItem in microserviceItems)
            {
                // Union removes duplicates, so a job name shared by two enabled services appears
                // once, in first-seen order.
                toReturn = toReturn.Union(MicroserviceConfigCache.GetSyncJobNamesByServiceItemId(_enabledItem.ServiceId)).ToList();
            }
            return toReturn;
        }

        /// <summary>
        /// Rebuilds the full enabled list on every call.
        /// </summary>
        public static bool IsServiceEnabled(int scopeType, int scopeId, int serviceItemId)
            => GetEnabledMicroserviceItems(scopeType, scopeId).Any(x => x.ServiceId == serviceItemId);

        public static List<MicroserviceInfo> GetEnabledMicroserviceItems(int scopeType, int scopeId)
            => GetAllMicroserviceItemsInfo(scopeType, scopeId).Where(x => x.isEnabled).ToList();

        /// <summary>
        /// Matches the job name by exact, case-sensitive string comparison.
        /// </summary>
        public static bool IsEnabledForSync(int scopeType, int scopeId, string syncJobType)
            => GetAllSyncJobNamesForsync(scopeType, scopeId).Contains(syncJobType);

        /// <summary>
        /// By default this only logs the names of the services being activated.
        /// </summary>
        public virtual void OnActivatingService(int scopeType, int scopeId, List<MicroserviceInfo> services)
        {
            Log.Info($"Activating :" + string.Join(",", services.Select(x => x.DisplayName)));
        }

        public virtual void OnDeActivatingService(int scopeType, int scopeId, List<MicroserviceInfo> services)
        {

        }
    }
}
