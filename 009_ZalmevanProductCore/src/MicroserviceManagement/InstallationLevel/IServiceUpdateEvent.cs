using System.Collections.Generic;

namespace Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel
{
    /// <summary>
    /// A class told when microservices are activated or deactivated (ServiceStatus creates one
    /// instance of each implementing class per notification).
    /// </summary>
    public interface IServiceUpdateEvent
    {
        void OnActivatingServices(List<int> serviceIds);
        void OnDeActivatingServices(List<int> serviceIds);
    }
}
