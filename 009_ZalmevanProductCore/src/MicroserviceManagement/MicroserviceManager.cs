/*
 * Keeps the microservice license state in one cached object, which tracks enabled services per
 * scope and installed services for the installation, and changes it through a read, change and
 * write-back cycle. After enabling or disabling services for a scope, every implementation of
 * MicroServiceDelegatedFeaturesLookup is notified. Install and uninstall requests call the
 * ServiceStatus hooks instead. The class also reads a per-request MicroserviceContext from a JSON
 * request header. It also builds an NHibernate criterion from the microservice delegation rules.
 */
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.ProductCore.MicroserviceManagement.Resource;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Zalmevan.ProductCore.MicroserviceManagement
{
    public class MicroserviceManager
    {
        /// <summary>
        /// Single cache key under which the whole MicroserviceLicenseDetail is stored, so every
        /// change rewrites the full object.
        /// </summary>
        const string cacheKey = "Computed-MicroserviceItem-License";
        /// <summary>
        /// Always returns true; failures inside the post-update notifications are logged, not
        /// reported. Example: scopeType 1, scopeId 5, ids [3,7], toEnable true leaves 3 and 7 in
        /// the set for scope (1,5); with false they are removed.
        /// </summary>
        public static bool EnableMicroserviceItems(int scopeType, int scopeId, List<int> serviceIds, bool toEnable = true)
        {
            Log.Info($"Enabling Microservices - {string.Join(",", serviceIds.Select(x => MicroserviceConfigCache.GetMicroserviceById(x).DisplayName))}  : {toEnable}");
            var cache = GetMicroserviceLicenses();
            // Creates the nested scopeType and scopeId levels on first use so the indexing below
            // never meets a missing key.
            if (!cache.enabledServiceByScopeId.ContainsKey(scopeType))
                cache.enabledServiceByScopeId[scopeType] = new Dictionary<int, HashSet<int>>();
            if (!cache.enabledServiceByScopeId[scopeType].ContainsKey(scopeId))
                cache.enabledServiceByScopeId[scopeType][scopeId] = new HashSet<int>();
            var changedServices = new List<MicroserviceInfo>();
            foreach (var serviceId in serviceIds)
            {
                // isEnabled is set on the object returned by DeepCopy, and that object is what the
                // lookup handlers receive.
                var micsroserviceInfo = MicroserviceConfigCache.GetMicroserviceById(serviceId).DeepCopy();
                micsroserviceInfo.isEnabled = toEnable;
                changedServices.Add(micsroserviceInfo);

                // The id is removed first in both modes, so disabling ends here and enabling
                // re-adds it once.
                while (cache.enabledServiceByScopeId[scopeType][scopeId].Remove(micsroserviceInfo.ServiceId)) { }

                if (toEnable)
                    cache.enabledServiceByScopeId[scopeType][scopeId].Add(micsroserviceInfo.ServiceId);
            }
            // Stores the updated licenses before notifying, so handlers run after the new state
            // has been written to the cache.
            UpdateMicroserviceLicenses(cache);
            ExcecutePostLicenseupdate(scopeType, scopeId, changedServices, toEnable);
            return true;
        }

        public static void ServicesInstallRequest(List<int> services) => UpdateInstalledServices(services, true);

        public static void ServicesUnInstallRequest(List<int> services) => UpdateInstalledServices(services, false);

        /// <summary>
        /// Changes only the installation-wide installedServices, not the per-scope sets, and then
        /// runs the ServiceStatus activation or deactivation hook for the same ids.
        /// </summary>
        internal static void UpdateInstalledServices(List<int> serviceIds, bool toEnable)
        {
            Log.Info($"Enabling Microservices - {string.Join(",", serviceIds.Select(x => MicroserviceConfigCache.GetMicroserviceById(x).DisplayName))}  : {toEnable}");
            var cache = GetMicroserviceLicenses();

            foreach (var serviceId in serviceIds)
            {
                if (toEnable)
                    cache.installedServices.Add(serviceId);
                else
                    cache.installedServices.Remove(serviceId);
            }
            UpdateMicroserviceLicenses(cache);

            if (toEnable)
                ServiceStatus.OnActivatingServices(serviceIds);
            else
                ServiceStatus.OnDeActivatingServices(serviceIds);
        }

        /// <summary>
        /// Returns a fresh empty detail when nothing is cached yet; every caller that changes the
        /// result writes it back through UpdateMicroserviceLicenses.
        /// </summary>
        internal static MicroserviceLicenseDetail GetMicroserviceLicenses()
        {
            return CacheManager.Get<MicroserviceLicenseDetail>(cacheKey) ?? new MicroserviceLicenseDetail();
        }

        private static void UpdateMicroserviceLicenses(MicroserviceLicenseDetail cache)
        {
            CacheManager.Put(cacheKey, cache, true);
        }

        /// <summary>
        /// Any exception is caught and logged, so the already stored license change stays. Because
        /// the try wraps the loop, a throwing handler skips the handlers after it.
        /// </summary>
        private static void ExcecutePostLicenseupdate(int scopeType, int scopeId, List<MicroserviceInfo> services, bool enabled)
        {
            try
            {
                // Each implementing type is created anew through its parameterless constructor for
                // every notification; no instance is kept between calls.
                var types = InterfaceUtil.GetImplementedClasses(typeof(MicroServiceDelegatedFeaturesLookup));
                foreach (var agrType in types)
                {
                    if (enabled)
                        ((MicroServiceDelegatedFeaturesLookup)Activator.CreateInstance(agrType)).OnActivatingService(scopeType, scopeId, services);
                    else
                        ((MicroServiceDelegatedFeaturesLookup)Activator.CreateInstance(agrType)).OnDeActivatingService(scopeType, scopeId, services);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Same path as enabling, with toEnable false, so the ids are removed from the scope's set
        /// and handlers get OnDeActivatingService.
        /// </summary>
        internal static bool DisableMicroserviceItems(int scopeType, int scopeId, List<int> serviceIds)
        {
            return EnableMicroserviceItems(scopeType, scopeId, serviceIds, false);
        }

        /// <summary>
        /// When "default.service" is configured and the scope has no enabled items, it enables each
        /// listed id that exists in the config cache, one call per id; otherwise it enables only
        /// the given serviceId.
        /// </summary>
        [Obsolete("It is for dev patch, need to remove for production")]
        public static void Test(int scopeType, int scopeId, int serviceId)
        {
            ExceptionUtil.Try(() =>
            {
                Log.Info("Microservice Manager . Test Invoke");
                if (AppEnvironment.AppConfig.IsDevMode || AppEnvironment.AppConfig.HasConfig("unifiedMagicKey") || true)
                {
                    if (AppEnvironment.AppConfig.HasConfig("default.service") && !MicroServiceDelegatedFeaturesLookup.GetEnabledMicroserviceItems(scopeType, scopeId).Any())
                    {
                        // The setting is read as comma-separated integers, for example "3,7" gives
                        // 3 and 7.
                        var serviceIds = AppEnvironment.AppConfig.ReadConfig<string>("default.service").Split(',').Select(x => Convert.ToInt32(x));
                        foreach (var service in MicroserviceConfigCache.GetAllMicroservices())
                        {
                            if (serviceIds.Contains(service.ServiceId))
                            {
                                EnableMicroserviceItems(scopeType, scopeId, new List<int>() { service.ServiceId });
                            }

                        }
                    }
                    else
                    {
                        EnableMicroserviceItems(scopeType, scopeId, new List<int>() { serviceId });
                    }
                }

            });
        }

        /// <summary>
        /// Acts only when a default installation product is configured and no service is currently
        /// enabled. It then adds the default product and any sub-products to installedServices.
        /// Unlike UpdateInstalledServices, it does not call the ServiceStatus activation hook.
        /// </summary>
        public static void TryEnableDefaultInstallationProductIds()
        {
            try
            {
                Log.Info("TryEnableDefaultInstallationProductIds");
                if (MicroserviceConfigCache.defaultProductInstallationInfo != null)
                {
                    var serviceStatus = ServiceStatus.CurrentStatus();
                    if (serviceStatus.Any(x => x.isEnabled) == false)
                    {
                        var cache = GetMicroserviceLicenses(); ;
                        cache.installedServices.Add(MicroserviceConfigCache.defaultProductInstallationInfo.DefaultInstallationProductId);
                        if (MicroserviceConfigCache.defaultProductInstallationInfo.subProductIds != null)
                        {
                            foreach (var subProduct in MicroserviceConfigCache.defaultProductInstallationInfo.subProductIds)
                            {
                                cache.installedServices.Add(subProduct);
                            }
                        }
                        UpdateMicroserviceLicenses(cache);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Marks services as installed only when none is enabled: the "default.service" ids when
        /// that setting exists, otherwise every root product from the config cache.
        /// </summary>
        [Obsolete("It is for dev patch, need to remove for production")]
        public static void TestInstallService()
        {
            ExceptionUtil.Try(() =>
            {
                Log.Info("TestInstallService Invoke");
                if (AppEnvironment.AppConfig.IsDevMode || AppEnvironment.AppConfig.HasConfig("unifiedMagicKey") || true)
                {
                    var currentServiceStatus = ServiceStatus.CurrentStatus();
                    if (AppEnvironment.AppConfig.HasConfig("default.service") && !currentServiceStatus.Any(x => x.isEnabled))
                    {
                        var serviceIds = AppEnvironment.AppConfig.ReadConfig<string>("default.service").Split(',').Select(x => Convert.ToInt32(x));
                        var cache = GetMicroserviceLicenses(); ;
                        foreach (var serviceId in serviceIds)
                        {
                            cache.installedServices.Add(serviceId);

                        }
                        UpdateMicroserviceLicenses(cache);
                    }
                    else
                    {
                        // enable the root products if there is no license already installed
                        var serviceIds = MicroserviceConfigCache.GetAllMicroservices().Where(x => x.isRootProduct).Select(x => x.ServiceId).ToList();

                        if (!currentServiceStatus.Any(x => x.isEnabled))
                        {
                            var cache = GetMicroserviceLicenses(); ;
                            foreach (var serviceId in serviceIds)
                            {
                                cache.installedServices.Add(serviceId);

                            }
                            UpdateMicroserviceLicenses(cache);
                        }
                    }
                }

            });
        }

        /// <summary>
        /// Never returns null: a missing or empty header, or a failure to parse it, gives a default
        /// MicroserviceContext.
        /// </summary>
        public static MicroserviceContext GetData()
        {
            try
            {
                var httpContext = HttpContextAccessorProxy.GetCurrentContext();
                var route = ExceptionUtil.JustTry(() =>
                {
                    return httpContext.Request.Headers[HeaderName].ToString();
                });
                // JustTry guards the header read, for example when there is no current HTTP
                // context, and a null result falls back to the default context.
                if (route == null || route.IsNullOrEmpty())
                {
                    return new MicroserviceContext();
                }
                else
                {
                    // The header value is the whole context serialized as JSON.
                    MicroserviceContext result = JsonConvert.DeserializeObject<MicroserviceContext>(route);
                    return result;
                }
            }
            catch (Exception ex)
            {
                {
                    // Logs the raw header value before the exception, so the input that failed to
                    // parse can be inspected.
                    var httpContext = HttpContextAccessorProxy.GetCurrentContext();
                    Log.Error(ExceptionUtil.JustTry(() =>
                    {
                        return httpContext.Request.Headers[HeaderName].ToString();
                    }));
                }
                Log.Exception(ex);
                return new MicroserviceContext();
            }
        }
        static string HeaderName = "ZalmeVan-PortalData";

        static string[] knownUrls = new string[] { "api/appEnvironment/loadStatus", "office365/init/hasSetupFinished" };

        /// <summary>
        /// Keyed by string, then by int, holding profile details; ResetManagementDetailCache swaps
        /// in an empty dictionary rather than clearing the existing one.
        /// </summary>
        static Dictionary<string, Dictionary<int, List<ManagementProfileDetail>>> DelegationProfileDetailForProductIds = new Dictionary<string, Dictionary<int, List<ManagementProfileDetail>>>();

        public static void ResetManagementDetailCache() => DelegationProfileDetailForProductIds
                = new Dictionary<string, Dictionary<int, List<ManagementProfileDetail>>>();

        /// <summary>
        /// Looks the delegation up among the profile details for the product ids of the current
        /// MicroserviceContext, and returns an empty list when there are none or the delegationId
        /// is absent.
        /// </summary>
        internal static List<ManagementProfileDetail> GetAppliedDelegationDetailForProductIds(long userId, int delegationId)
        {
            try
            {
                var context = DelegationContext.GetCurrentContext();
                var productIdAsString = Zalmevan.ProductCore.Essentials.CallContext.MicroserviceContext.GetCurrentContext().GetProductIdsHashString();
                var productIds = Zalmevan.ProductCore.Essentials.CallContext.MicroserviceContext.GetCurrentContext().productIds;

                var appliedPermissions = MicroServiceDelegatedFeaturesLookup.GetDelegationProfileDetailForProductIds(productIds);

                // The details are keyed by delegation id.
                if (appliedPermissions != null && appliedPermissions.Any())
                    if (appliedPermissions.ContainsKey(delegationId))
                        return appliedPermissions[delegationId];
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw ex;
            }
            return new List<ManagementProfileDetail>();
        }

        /// <summary>
        /// Returns a Conjunction of the rules that DelegationRuleManager adds for type T; the
        /// session only supplies the criteria object it needs.
        /// </summary>
        public static NHibernate.Criterion.ICriterion GetMicroserviceDelegationRuleAsCriterion<T>() where T : class
        {
            Conjunction junction = new Conjunction();
            bool anyRuleAdded = false;
            using (var session = DBService.GetSession())
            {
                var criteria = session.CreateCriteria<T>();
                DelegationRuleManager.UpdateDelegationRulesForMicroservices(criteria, junction, ref anyRuleAdded);
            }
            if (anyRuleAdded)
            {
                return junction;
            }
            else
            {
                // With no rules, the "1=1" SQL makes the conjunction always true, so a caller
                // adding it to a query keeps every row.
                junction.Add(Expression.Sql("1=1"));
                anyRuleAdded = true;
                return junction;

            }
        }
    }
}
