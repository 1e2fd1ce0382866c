/*
 * Reports and changes which microservices are active by comparing the cached microservice list
 * with the installed services in the license. CurrentStatus returns copies flagged as enabled
 * where installed. UpdateServiceStatuses compares a desired list against installed ids and sends
 * install and uninstall requests. Activating services starts plugins not yet initialized, reloads
 * cache loaders that opt in, and then notifies each IServiceUpdateEvent implementation. By default
 * a service also counts as enabled when its root product is installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.OnDemandAction;
using Zalmevan.ProductCore.MicroserviceManagement.Data;

namespace Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel
{
    public abstract class ServiceStatus
    {
        public static List<MicroserviceInfo> CurrentStatus()
        {
            var license = MicroserviceManager.GetMicroserviceLicenses();
            var result = new List<MicroserviceInfo>();
            foreach (var serviceConfig in MicroserviceConfigCache.GetAllMicroservices())
            {
                // Copying keeps the isEnabled change out of the cached entries. Uninstalled
                // services keep whatever isEnabled value the cache holds.
                var clone = serviceConfig.DeepCopy();
                if (license.installedServices.Contains(clone.ServiceId))
                    clone.isEnabled = true;
                result.Add(clone);
            }
            return result;
        }

        public static void OnActivatingServices(List<int> serviceIds)
        {
            // Nothing runs, not even update events, unless at least one id is not preload-enabled.
            if (serviceIds.Any(x => MicroserviceConfigCache.GetMicroserviceById(x).isPreLoadEnabled == false)) LoadProductConfigCache(serviceIds);
        }

        public static void LoadProductConfigCache(List<int> serviceIds)
        {
            var pluginList = new List<string>();

            foreach (var serviceId in serviceIds)
            {
                var serviceConfig = MicroserviceConfigCache.GetMicroserviceById(serviceId);

                // Collects each plugin name once, and only for plugins PluginManager has not
                // initialized yet.
                if (!pluginList.Contains(serviceConfig.pluginName))
                {
                    if (!PluginManager.InitializedPlugins.Contains(serviceConfig.pluginName))
                    {
                        pluginList.Add(serviceConfig.pluginName);
                    }
                }
            }
            Log.Info($"Plugins that need to be initialized :{pluginList.Count};({pluginList.Join(",")})");

            if (pluginList.Any()) PluginManager.InitializePlugins(true, true, pluginList);

            //invoking service activation event
            Log.Info("cache reloading invoke.");
            foreach (var context in OnDemandInitializer.EnumerateQueue())
            {
                // Only loaders implementing IMicroserviceEnabledOnDemandInitializer are reloaded.
                // A failure is logged and the remaining loaders still run.
                if (typeof(IMicroserviceEnabledOnDemandInitializer).IsAssignableFrom(context.cacheLoaderType))
                {
                    try
                    {
                        Log.Info("reloading cache loader :" + context.cacheLoaderType.Name + " Unique Id :" + context.uniqueId);
                        OnDemandInitializer.LazyLoad(context.cacheLoaderType, context);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        //ignored
                    }
                }
            }

            // Each implementing type is created anew on every call through
            // Activator.CreateInstance, so it needs a public parameterless constructor.
            var updaters = InterfaceUtil.GetImplementedClasses(typeof(IServiceUpdateEvent));
            foreach (var updater in updaters)
            {
                ((IServiceUpdateEvent)Activator.CreateInstance(updater)).OnActivatingServices(serviceIds);
            }
        }

        public static void OnDeActivatingServices(List<int> serviceIds)
        {
            // Uses the same gate as activation, and here it only sends deactivation events.
            if (serviceIds.Any(x => MicroserviceConfigCache.GetMicroserviceById(x).isPreLoadEnabled == false))
            {
                var updaters = InterfaceUtil.GetImplementedClasses(typeof(IServiceUpdateEvent));
                foreach (var updater in updaters)
                {
                    ((IServiceUpdateEvent)Activator.CreateInstance(updater)).OnDeActivatingServices(serviceIds);
                }
            }
        }

        public static void UpdateServiceStatuses(List<MicroserviceInfo> services)
        {
            var newlyInstalls = new List<MicroserviceInfo>();
            var uninstalls = new List<MicroserviceInfo>();
            var serviceList = MicroserviceManager.GetMicroserviceLicenses().installedServices;

            // Example: installed {1,2}, input has 2 disabled and 3 enabled. That gives uninstall
            // [2] and install [3]. Service 1 is not in the input, so it is left alone.
            foreach (var service in services)
            {
                if (service.isEnabled && !serviceList.Contains(service.ServiceId))
                {
                    newlyInstalls.Add(service);
                }
                if (!service.isEnabled && serviceList.Contains(service.ServiceId))
                {
                    uninstalls.Add(service);
                }
            }

            if (newlyInstalls.Any()) MicroserviceManager.ServicesInstallRequest(newlyInstalls.Select(x => x.ServiceId).ToList());
            if (uninstalls.Any()) MicroserviceManager.ServicesUnInstallRequest(uninstalls.Select(x => x.ServiceId).ToList());
        }

        /// <summary>
        /// Example: service 7 with RootProductId 2 and license {2} returns true by default, and
        /// false when considerRootProductEnabled is false.
        /// </summary>
        public static bool IsEnabled(int serviceItemId, bool considerRootProductEnabled = true)
        {
            var license = MicroserviceManager.GetMicroserviceLicenses();

            if (license.installedServices.Contains(serviceItemId)) return true;

            if (considerRootProductEnabled)
            {
                var info = MicroserviceConfigCache.GetMicroserviceById(serviceItemId);
                return license.installedServices.Contains(info.RootProductId);
            }
            return false;
        }

        /// <summary>
        /// Returns the first root product among the plugin's service ids, or null if there is none.
        /// </summary>
        public static MicroserviceInfo GetRootProductInfo(string pluginName)
        {
            var pluginIds = MicroserviceConfigCache.GetServiceIdsByPlugin(pluginName);
            foreach (var pluginId in pluginIds)
            {
                var info = MicroserviceConfigCache.GetMicroserviceById(pluginId);
                if (info.isRootProduct) return info;
            }
            return null;
        }

        public static bool IsPluginAllowedToLoad(string pluginName)
        {
            var pluginIds = MicroserviceConfigCache.GetServiceIdsByPlugin(pluginName);
            // A plugin with no service ids is not subject to licensing and always loads.
            var notLicensingPlugin = !pluginIds.Any();

            if (notLicensingPlugin) return true;
            foreach (var pluginId in pluginIds)
            {
                if (ServiceStatus.IsEnabled(pluginId) || MicroserviceConfigCache.GetMicroserviceById(pluginId).isPreLoadEnabled) return true;
            }
            return false;
        }

        protected ServiceStatus()
        {
        }
    }
}
