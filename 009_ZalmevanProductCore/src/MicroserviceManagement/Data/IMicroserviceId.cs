namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    /// <summary>
    /// A row or config that belongs to one microservice, named by its service id.
    /// </summary>
    public interface IMicroserviceId
    {
        int ServiceId { get; set; }
    }
}
