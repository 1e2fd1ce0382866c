/*
 * Plain settable record holding a sequence id and a delegation role id for one service.
 */
namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    class MicroserviceSidebarConfig : IMicroserviceId
    {
        public int ServiceId { get; set; }
        public int SeqId { get; set; }
        public int DelegationRoleId { get; set; }
    }
}
