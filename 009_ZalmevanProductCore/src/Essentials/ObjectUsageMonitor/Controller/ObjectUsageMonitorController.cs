/*
 * Exposes two POST endpoints under api/objectUsageMonitor. One rebuilds the monitor configuration
 * by clearing its cache and then initializing it for a module and config directory. The other
 * starts an automatic update of usage monitoring, passing false.
 */
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Operation;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Controller
{
    [Route("api/objectUsageMonitor")]
    [ApiController]
    public class ObjectUsageMonitorController : ControllerBase
    {
        [HttpPost]
        [Route("initialize")]
        public string Initialize(ModulesEnum module, string configDirectory, bool isStartUpInitialize)
        {
            // Unloading comes first so that Initialize always runs against a cleared cache; keep
            // this order.
            ObjectUsageMonitorConfig.UnloadCache();
            ObjectUsageMonitorConfig.Initialize(module, configDirectory, isStartUpInitialize);
            return "Object usage monitor initialized";
        }
        [HttpPost]
        [Route("triggerAutoUpdate")]
        public string AutoUpdateObjectUsageMonitoringInfo()
        {
            ObjectUsageMonitoringOperations.AutoUpdateObjectUsageMonitoring(false);
            return "AutoUpdate ObjectUsageMonitoring triggered";
        }
    }
}
