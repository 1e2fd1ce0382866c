namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    /// <summary>
    /// Marks an on-demand cache loader that is loaded again when a microservice is activated
    /// (ServiceStatus reloads only the queued loaders that carry this mark).
    /// </summary>
    public interface IMicroserviceEnabledOnDemandInitializer
    {
    }
}
