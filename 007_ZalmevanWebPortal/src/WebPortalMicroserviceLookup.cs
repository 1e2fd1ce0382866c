/*
 * Calls StaticDataController.ResetData whenever services are activated or deactivated, ignoring
 * which service ids are passed.
 */
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.WebPortal.Controllers;

namespace Zalmevan.WebPortal
{
    public class WebPortalMicroserviceLookup : IServiceUpdateEvent
    {
        public void OnActivatingServices(List<int> serviceIds) => StaticDataController.ResetData();
        public void OnDeActivatingServices(List<int> serviceIds) => StaticDataController.ResetData();
    }
}
