namespace Zalmevan.ProductCore.MicroserviceManagement
{
    /// <summary>
    /// The microservices by their service id (MicroserviceInfo.ServiceId): 1 is Office 365, as the
    /// callers test it. Core is the product itself, under no module; its
    /// number also serves as the id of the data sync store of tasks.
    /// </summary>
    public enum MicroserviceType
    {
        Core = 0,
        O365 = 1
    }
}
