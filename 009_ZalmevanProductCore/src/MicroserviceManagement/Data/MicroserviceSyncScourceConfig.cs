/*
 * Plain settable record pairing a service id with a sync job name.
 */
namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    class MicroserviceSyncScourceConfig : IMicroserviceId
    {
        public int ServiceId { get; set; }
        public string SyncJobName { get; set; }
    }
}
